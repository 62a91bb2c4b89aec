/*
 * Binds the mod's settings to the BepInEx config file and records each bound entry in Entries.
 * General settings are bound in the constructor, and features bind their own Enabled flag through
 * BindEnabled. Refresh mirrors VerboseLogging and MaxFailures into properties; it runs at
 * construction and again whenever either entry changes. The two probe settings are read only once.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace SelriVo
{
    // Configuração do mod em um lugar só. Cada feature declara "<seção>.Enabled" via BindEnabled.
    public sealed class Cfg
    {
        /// <summary>
        /// Serves both as the default and as the floor that Refresh enforces for MaxFailures.
        /// </summary>
        public const int MinMaxFailures = 50;

        private readonly ConfigFile _file;
        private readonly ManualLogSource _log;
        private readonly ConfigEntry<bool> _verboseLogging;
        private readonly ConfigEntry<int> _maxFailures;
        /// <summary>
        /// Keeps bind order; the Contains check in Bind stops the same entry from being added a
        /// second time.
        /// </summary>
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public IReadOnlyList<ConfigEntryBase> Entries => _entries;

        // General.ProbeEnabled: ferramenta de medição que grava um CSV
        // em BepInEx/selrivo-probe.csv (frame/RAM/projéteis/dano).
        public ConfigEntry<bool> ProbeEnabledEntry { get; }

        // Lidas uma vez na criação: só mudam com o jogo reiniciado.
        public bool ProbeEmptyHook { get; }
        public int ProbeAutoWindowSeconds { get; }

        public bool VerboseLogging { get; private set; }
        public int MaxFailures { get; private set; }

        public Cfg(ConfigFile file, ManualLogSource log)
        {
            _file = file;
            _log = log;

            _verboseLogging = Bind("General", "VerboseLogging", false,
                "Logs extras de depuração no LogOutput.log. Deixe desligado no dia a dia: log verboso custa FPS.");
            _maxFailures = Bind("General", "MaxFailures", MinMaxFailures,
                $"Quantos erros uma feature pode ter antes de se desligar sozinha para proteger a partida. Mínimo {MinMaxFailures}.");
            ProbeEnabledEntry = Bind("General", "ProbeEnabled", false,
                "Ferramenta de medição de desempenho: grava tempo de frame, RAM, projéteis e dano em BepInEx/selrivo-probe.csv. Só para testes; desligada não custa nada. Não muda o jogo.");
            ProbeEmptyHook = Bind("General", "ProbeEmptyHook", false,
                "Teste do Probe: adiciona um hook vazio para medir quanto custa um hook sozinho. Exige reiniciar o jogo.").Value;
            // A negative value becomes 0 through Math.Max.
            ProbeAutoWindowSeconds = Math.Max(0, Bind("General", "ProbeAutoWindowSeconds", 30,
                "Probe: mede sozinho durante a run em janelas de X segundos (cada janela vira uma linha no CSV e no log). 0 = só com os comandos selrivo_probe_*. Exige reiniciar o jogo.").Value);

            // Subscribed before the first Refresh, so later edits to either entry also update the
            // cached properties.
            _verboseLogging.SettingChanged += delegate { Refresh(); };
            _maxFailures.SettingChanged += delegate { Refresh(); };
            Refresh();
        }

        // Feature recém-chegada nasce DESLIGADA. A descrição avisa que mudar aqui
        // vale a partir do próximo evento ou estágio.
        public ConfigEntry<bool> BindEnabled(string section, string summary = null, bool defaultValue = false)
        {
            // The fixed sentence is appended to any summary; when no summary is given, a default
            // text is used instead.
            return Bind(section, "Enabled", defaultValue,
                (summary ?? "Liga esta feature.") +
                " Liga/desliga na hora; o efeito vale a partir do próximo evento ou estágio.");
        }

        // Idempotente: a mesma entrada não é registrada duas vezes.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = _file.Bind(section, key, defaultValue, description);
            if (!_entries.Contains(entry)) _entries.Add(entry);
            return entry;
        }

        private void Refresh()
        {
            VerboseLogging = _verboseLogging.Value;

            int value = _maxFailures.Value;
            // For example, a value of 10 is logged, replaced by 50 and written back to the entry.
            // That write raises SettingChanged and runs Refresh again, which now reads 50 and
            // changes nothing.
            if (value < MinMaxFailures)
            {
                _log.LogWarning($"General.MaxFailures={value} inválido (mínimo {MinMaxFailures}); usando {MinMaxFailures}.");
                value = MinMaxFailures;
                _maxFailures.Value = value;
            }
            MaxFailures = value;
        }
    }
}
